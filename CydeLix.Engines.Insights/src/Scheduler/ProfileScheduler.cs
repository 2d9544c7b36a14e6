using System.Text;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Insights.Profiles;

namespace CydeLix.Engines.Insights.Scheduler;

/// <summary>
/// Glue between a <see cref="ProfileSchedule"/> and the real registered task: writes the task definition as a
/// compact XML file (no window, <c>IgnoreNew</c>, runs as the current user), registers it via
/// <c>schtasks /Create /XML</c>, and reads back its real next/last-run times. Windows owns the timing.
/// </summary>
public sealed class ProfileScheduler
{
    /// <summary>
    /// Applies to every schtasks call. Translate's "20 seconds" message must be kept in step with
    /// this value.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private readonly ISchtasksRunner _runner;
    private readonly ISystemProbe _probe;
    private readonly string _scratchDir;

    public ProfileScheduler(ISchtasksRunner runner, ISystemProbe probe, string? scratchDir = null)
    {
        _runner = runner;
        _probe = probe;
        // Defaults to the system temp folder. Task XML files are written here and deleted after
        // use.
        _scratchDir = scratchDir ?? Path.GetTempPath();
    }

    /// <summary>The current user's SID (for a task's <c>Principal</c>, so it runs as me, not SYSTEM), or null on failure.</summary>
    private static string? CurrentUserSid()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            // User can be null, for example for some anonymous tokens; that case also yields null.
            return identity.User?.Value;
        }
        catch { return null; }
    }

    /// <summary>Registers the schedule with Windows Task Scheduler and returns the schedule with its real
    /// next-run/last-run times filled in. A <c>schtasks</c> failure becomes an <see cref="RpcException"/>
    /// with a message already phrased for a person.</summary>
    public async Task<ProfileSchedule> ScheduleAsync(string profileId, ProfileSchedule schedule, CancellationToken ct)
    {
        var xml = Schtasks.TaskXml(profileId, schedule, _probe.ExePath, CurrentUserSid());
        string path;
        try
        {
            Directory.CreateDirectory(_scratchDir);
            // A GUID in the file name keeps concurrent schedules for the same profile from
            // overwriting each other's XML.
            path = Path.Combine(_scratchDir, $"task-{profileId}-{System.Guid.NewGuid():N}.xml");
            // UnicodeEncoding(false, true) writes little-endian UTF-16 with a BOM, matching the
            // encoding the XML header declares.
            await File.WriteAllTextAsync(path, xml, new UnicodeEncoding(false, true), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            throw new RpcException(RpcErrorCodes.InternalError, "The schedule could not be created: the task definition could not be written (" + ex.Message + ").");
        }

        ProcessOutput created;
        try
        {
            created = await _runner.RunAsync(Schtasks.CreateFromXmlArguments(profileId, path), Timeout, ct).ConfigureAwait(false);
        }
        finally
        {
            // The XML file is removed even when the run throws or is cancelled. A failed delete
            // must not hide the result of the create.
            try { File.Delete(path); } catch { /* best-effort */ }
        }

        if (created.ExitCode != 0)
            throw Translate("The schedule could not be created", created);

        // Read it back. null (query failed / unexpected field set) is fine — we still return the schedule.
        var queried = await QueryAsync(profileId, ct).ConfigureAwait(false);
        // A disabled schedule reports no next run even if the scheduler lists one. A failed query
        // keeps the last-run time already stored.
        return schedule with
        {
            NextRunUtc = schedule.Enabled ? queried?.NextRunUtc : null,
            LastRunUtc = queried?.LastRunUtc ?? schedule.LastRunUtc,
        };
    }

    /// <summary>Removes a profile's registered task. A task that doesn't exist counts as removed; any other
    /// <c>schtasks</c> failure becomes an <see cref="RpcException"/>.</summary>
    public async Task UnscheduleAsync(string profileId, CancellationToken ct)
    {
        var output = await _runner.RunAsync(Schtasks.DeleteArguments(profileId), Timeout, ct).ConfigureAwait(false);
        // A missing task counts as already removed, which makes unscheduling safe to repeat.
        if (output.ExitCode != 0 && !Schtasks.IsNotFound(output))
            throw Translate("The schedule could not be removed", output);
    }

    /// <summary>Re-queries the registered task and returns its real next/last-run times, or <c>null</c>
    /// if the query failed.</summary>
    public async Task<Schtasks.QueryResult?> QueryAsync(string profileId, CancellationToken ct)
    {
        try
        {
            var output = await _runner.RunAsync(Schtasks.QueryArguments(profileId), Timeout, ct).ConfigureAwait(false);
            if (output.ExitCode != 0) return null;
            return Schtasks.ParseQueryList(output.StdOut);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Debug($"schtasks query for {profileId} failed: {ex.Message}");
            return null;
        }
    }

    private static RpcException Translate(string what, ProcessOutput output)
    {
        // Access denied is checked first, so it wins over a timeout or the raw error text.
        if (Schtasks.IsAccessDenied(output))
            return RpcException.NeedsElevation("Scheduling this profile");
        if (output.TimedOut)
            return new RpcException(RpcErrorCodes.InternalError, what + ": Windows Task Scheduler did not respond within 20 seconds.");
        return new RpcException(RpcErrorCodes.InternalError, what + ": " + Schtasks.SummarizeError(output));
    }
}
