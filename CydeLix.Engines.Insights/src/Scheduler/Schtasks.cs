using System.Security;
using System.Text;
using CydeLix.Engines.Insights.Profiles;

namespace CydeLix.Engines.Insights.Scheduler;

/// <summary>
/// Pure <c>schtasks.exe</c> glue: argv builders, task XML, output parsing and error translation.
/// No I/O — easy to unit test with canned inputs. Tasks live under the <c>\CydeLix\</c> Task
/// Scheduler folder, one per profile: <c>\CydeLix\{profileId}</c>.
/// </summary>
public static class Schtasks
{
    /// <summary>The task-scheduler folder (shown in the Task Scheduler MMC under "CydeLix").</summary>
    public const string Folder = "CydeLix";

    /// <summary>
    /// Joins the folder and profile id with a single backslash, so "abc" becomes "CydeLix\abc";
    /// the profile id is used as given, with no escaping.
    /// </summary>
    public static string TaskName(string profileId) => Folder + "\\" + profileId;

    /// <summary>argv for <c>schtasks</c> to create a task from the XML file you wrote:
    /// <c>{ "/Create", "/TN", name, "/XML", xmlPath, "/F" }</c>.</summary>
    public static IReadOnlyList<string> CreateFromXmlArguments(string profileId, string xmlPath) =>
        new[] { "/Create", "/TN", TaskName(profileId), "/XML", xmlPath, "/F" };

    /// <summary>Task XML for a background schedule: no window, <c>IgnoreNew</c> overlap, runs as the current user with
    /// least privilege, on <paramref name="exePath"/> with <c>--run-profile {profileId}</c>. The start boundary is today's
    /// local date at the schedule's time (09:00 when the time can't be parsed). <c>Enabled</c> mirrors
    /// <c>schedule.Enabled</c>.</summary>
    public static string TaskXml(string profileId, ProfileSchedule schedule, string exePath, string? userSid, DateTime? nowLocal = null)
    {
        // Callers may pass a fixed clock so the start boundary is repeatable; otherwise the local
        // wall clock is used, because the scheduler reads StartBoundary without an offset.
        var now = nowLocal ?? DateTime.Now;
        // An unparseable time falls back to 09:00, the same default NormalizeTime uses for the /ST
        // argument.
        var time = ProfileStore.TryParseTime(schedule.Time, out var parsed) ? parsed : new TimeSpan(9, 0, 0);
        // Seconds are always zero. A date earlier today is fine: the boundary only anchors the
        // recurrence and does not stop later runs.
        var today = new DateTime(now.Year, now.Month, now.Day, time.Hours, time.Minutes, 0);
        // Invariant culture keeps the ISO digits and separators fixed, e.g. 2-digit months and the
        // literal 'T', whatever the user's locale.
        var startBoundary = today.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

        var sb = new StringBuilder();
        // The header declares UTF-16, so the file must be written as UTF-16 to match;
        // ScheduleAsync writes it with UnicodeEncoding.
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n");
        sb.Append("<Task version=\"1.4\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n");
        sb.Append("  <RegistrationInfo>\n    <Author>CydeLix</Author>\n");
        // Profile ids go through SecurityElement.Escape everywhere they land in the XML, so
        // characters like & or < cannot break the document.
        sb.Append($"    <Description>Runs the CydeLix profile \"{SecurityElement.Escape(profileId)}\" in the background (no window).</Description>\n  </RegistrationInfo>\n");
        sb.Append("  <Triggers>\n");
        // A frequency outside these five cases writes an empty Triggers element, so the task can
        // only be started on demand.
        switch (schedule.Frequency)
        {
            case ScheduleFrequency.Daily:
                sb.Append($"    <CalendarTrigger>\n      <StartBoundary>{startBoundary}</StartBoundary>\n      <Enabled>true</Enabled>\n      <ScheduleByDay>\n        <DaysInterval>1</DaysInterval>\n      </ScheduleByDay>\n    </CalendarTrigger>\n");
                break;
            case ScheduleFrequency.Weekly:
                // DayOfWeek is taken as 0 = Sunday through 6 = Saturday. Null falls to Monday and
                // values outside the range are clamped, so 9 becomes Saturday.
                sb.Append($"    <CalendarTrigger>\n      <StartBoundary>{startBoundary}</StartBoundary>\n      <Enabled>true</Enabled>\n      <ScheduleByWeek>\n        <DaysOfWeek>\n          <{XmlDayNames[Math.Clamp(schedule.DayOfWeek ?? 1, 0, 6)]} />\n        </DaysOfWeek>\n        <WeeksInterval>1</WeeksInterval>\n      </ScheduleByWeek>\n    </CalendarTrigger>\n");
                break;
            case ScheduleFrequency.Monthly:
                // Day of month is clamped to 1–31 and defaults to the 1st. Every month is listed,
                // so the task runs monthly rather than in selected months.
                sb.Append($"    <CalendarTrigger>\n      <StartBoundary>{startBoundary}</StartBoundary>\n      <Enabled>true</Enabled>\n      <ScheduleByMonth>\n        <DaysOfMonth>\n          <Day>{Math.Clamp(schedule.DayOfMonth ?? 1, 1, 31).ToString(System.Globalization.CultureInfo.InvariantCulture)}</Day>\n        </DaysOfMonth>\n        <Months>{AllMonths}</Months>\n      </ScheduleByMonth>\n    </CalendarTrigger>\n");
                break;
            case ScheduleFrequency.AtLogon:
                sb.Append("    <LogonTrigger>\n      <Enabled>true</Enabled>\n");
                // Without a SID the logon trigger has no UserId, so it is not tied to one account.
                if (userSid is not null) sb.Append($"      <UserId>{SecurityElement.Escape(userSid)}</UserId>\n");
                sb.Append("    </LogonTrigger>\n");
                break;
            case ScheduleFrequency.Idle:
                sb.Append("    <IdleTrigger>\n      <Enabled>true</Enabled>\n    </IdleTrigger>\n");
                break;
        }
        sb.Append("  </Triggers>\n");
        sb.Append("  <Principals>\n    <Principal id=\"Author\">\n");
        // With no SID the principal has no UserId; it still uses an interactive token at least
        // privilege and is never elevated.
        if (userSid is not null) sb.Append($"      <UserId>{SecurityElement.Escape(userSid)}</UserId>\n");
        sb.Append("      <LogonType>InteractiveToken</LogonType>\n      <RunLevel>LeastPrivilege</RunLevel>\n    </Principal>\n  </Principals>\n");
        sb.Append("  <Settings>\n");
        // IgnoreNew means that if a run is still going when the next trigger fires, the new run is
        // dropped instead of starting a second instance.
        sb.Append("    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\n");
        sb.Append("    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n");
        sb.Append("    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n");
        sb.Append("    <AllowHardTerminate>true</AllowHardTerminate>\n");
        // StartWhenAvailable lets a run that was missed while the machine was off start as soon as
        // it can.
        sb.Append("    <StartWhenAvailable>true</StartWhenAvailable>\n");
        sb.Append("    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>\n");
        // These idle settings match CreateArguments' /I 10: the machine must be idle for 10
        // minutes, and the scheduler waits up to an hour for that.
        sb.Append("    <IdleSettings>\n      <Duration>PT10M</Duration>\n      <WaitTimeout>PT1H</WaitTimeout>\n      <StopOnIdleEnd>false</StopOnIdleEnd>\n      <RestartOnIdle>false</RestartOnIdle>\n    </IdleSettings>\n");
        sb.Append("    <AllowStartOnDemand>true</AllowStartOnDemand>\n");
        // The task's own Enabled flag comes from the schedule, while every trigger stays enabled;
        // disabling the profile turns off the whole task.
        sb.Append($"    <Enabled>{(schedule.Enabled ? "true" : "false")}</Enabled>\n");
        sb.Append("    <Hidden>false</Hidden>\n");
        sb.Append("    <RunOnlyIfIdle>false</RunOnlyIfIdle>\n");
        sb.Append("    <WakeToRun>false</WakeToRun>\n");
        // A run that takes longer than 4 hours may be killed, because AllowHardTerminate is true.
        sb.Append("    <ExecutionTimeLimit>PT4H</ExecutionTimeLimit>\n");
        sb.Append("    <Priority>7</Priority>\n");
        sb.Append("  </Settings>\n");
        sb.Append("  <Actions Context=\"Author\">\n    <Exec>\n");
        sb.Append($"      <Command>{SecurityElement.Escape(exePath)}</Command>\n");
        // The profile id is passed unquoted after --run-profile, so an id containing spaces would
        // reach the program as more than one argument.
        sb.Append($"      <Arguments>--run-profile {SecurityElement.Escape(profileId)}</Arguments>\n");
        sb.Append("    </Exec>\n  </Actions>\n</Task>\n");
        return sb.ToString();
    }

    private const string AllMonths = "<January /><February /><March /><April /><May /><June /><July /><August /><September /><October /><November /><December />";
    private static readonly string[] XmlDayNames = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
    /// <summary>
    /// These are schtasks /D tokens indexed the same way as XmlDayNames, 0 = Sunday, so both
    /// builders pick the same day.
    /// </summary>
    private static readonly string[] DayNames = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };

    /// <summary>argv for <c>schtasks</c> to create the profile's task. Weekday/monthday are ignored for
    /// non-weekly/monthly frequencies. The program is quoted inside <c>/TR</c> (which schtasks treats as a
    /// single command string) so an install path with spaces survives.</summary>
    public static IReadOnlyList<string> CreateArguments(string profileId, ProfileSchedule schedule, string exePath)
    {
        // The /TR value is one string. The exe path is quoted to survive spaces, and the profile
        // id follows it unquoted.
        var args = new List<string> { "/Create", "/TN", TaskName(profileId), "/TR", "\"" + exePath + "\" --run-profile " + profileId };

        switch (schedule.Frequency)
        {
            case ScheduleFrequency.Daily:
                args.AddRange(new[] { "/SC", "DAILY", "/ST", NormalizeTime(schedule.Time) });
                break;
            case ScheduleFrequency.Weekly:
                args.AddRange(new[] { "/SC", "WEEKLY", "/D", DayNames[Math.Clamp(schedule.DayOfWeek ?? 1, 0, 6)], "/ST", NormalizeTime(schedule.Time) });
                break;
            case ScheduleFrequency.Monthly:
                args.AddRange(new[] { "/SC", "MONTHLY", "/D", Math.Clamp(schedule.DayOfMonth ?? 1, 1, 31).ToString(System.Globalization.CultureInfo.InvariantCulture), "/ST", NormalizeTime(schedule.Time) });
                break;
            case ScheduleFrequency.AtLogon:
                args.AddRange(new[] { "/SC", "ONLOGON" });
                break;
            case ScheduleFrequency.Idle:
                // /I gives the idle wait in minutes.
                args.AddRange(new[] { "/SC", "ONIDLE", "/I", "10" }); // idle for 10 minutes
                break;
        }

        args.AddRange(new[] { "/F", "/RL", "LIMITED" }); // overwrite existing; run as the current user, not elevated
        return args;
    }

    /// <summary>argv to delete the profile's task.</summary>
    public static IReadOnlyList<string> DeleteArguments(string profileId) =>
        new[] { "/Delete", "/TN", TaskName(profileId), "/F" };

    /// <summary>argv to query the task in key/value form so <see cref="ParseQueryList"/> sees timestamps.</summary>
    public static IReadOnlyList<string> QueryArguments(string profileId) =>
        new[] { "/Query", "/TN", TaskName(profileId), "/FO", "LIST", "/V" };

    /// <summary>argv to enable/disable the task in place.</summary>
    public static IReadOnlyList<string> ChangeEnabledArguments(string profileId, bool enabled) =>
        new[] { "/Change", "/TN", TaskName(profileId), enabled ? "/ENABLE" : "/DISABLE" };

    /// <summary>Normalizes a validated wall-clock time to the zero-padded <c>HH:mm</c> form <c>schtasks</c> wants
    /// for <c>/ST</c>. Validation is <see cref="ProfileStore.TryParseTime"/>'s; this is purely presentational,
    /// and an unparseable input falls back to 09:00 rather than throwing.</summary>
    public static string NormalizeTime(string time) =>
        ProfileStore.TryParseTime(time, out var parsed)
            ? parsed.ToString(@"hh\:mm", System.Globalization.CultureInfo.InvariantCulture)
            : "09:00";

    /// <summary>A parsed task record: the next trigger (UTC, already converted from local), the last run
    /// (UTC, same conversion), the reported status string (<c>Ready</c>/<c>Running</c>/<c>Disabled</c>), and
    /// whether the task is enabled.</summary>
    public sealed record QueryResult(DateTime? NextRunUtc, DateTime? LastRunUtc, string? Status, bool Enabled);

    /// <summary>Parses <c>schtasks /Query /FO LIST /V</c> (key/value) into a <see cref="QueryResult"/>. The
    /// timestamps arrive in the user's <i>local</i> time with no offset attached, so each is reinterpreted
    /// as local and converted to UTC. Dates like <c>Never</c>/<c>N/A</c> become <c>null</c> rather than garbage.</summary>
    public static QueryResult? ParseQueryList(string output, Func<DateTime>? nowLocal = null)
    {
        DateTime? next = null;
        DateTime? last = null;
        string? status = null;
        bool enabled = true;
        foreach (var rawLine in output.Split('\n'))
        {
            // Splitting on '\n' and then trimming '\r' handles CRLF output.
            var line = rawLine.TrimEnd('\r').Trim();
            var colon = line.IndexOf(':');
            // A colon at index 0 or no colon at all means there is no key. Only the first colon
            // splits the line, so times like 10:00:00 stay whole in the value.
            if (colon <= 0) continue;
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            // ??= keeps the first match, so a repeated key later in the output cannot overwrite an
            // earlier value.
            if (key.Equals("Next Run Time", StringComparison.OrdinalIgnoreCase)) next ??= ParseLocalTime(value);
            else if (key.Equals("Last Run Time", StringComparison.OrdinalIgnoreCase)) last ??= ParseLocalTime(value);
            else if (key.Equals("Status", StringComparison.OrdinalIgnoreCase)) status ??= value;
            else if (key.Equals("Scheduled Task State", StringComparison.OrdinalIgnoreCase) && value.Equals("Disabled", StringComparison.OrdinalIgnoreCase)) enabled = false;
        }

        // A task counts as disabled if either the Status field or the state field says so;
        // otherwise it is assumed enabled.
        if (status is not null && status.Equals("Disabled", StringComparison.OrdinalIgnoreCase)) enabled = false;
        return new QueryResult(next, last, status, enabled);
    }

    /// <summary>Converts a schtasks local-time string to UTC (the machine's local zone is assumed — schtasks
    /// doesn't attach an offset). Returns null for the blank/<c>Never</c>/<c>N/A</c>/<c>Disabled</c> sentinels and
    /// anything unparseable.</summary>
    private static DateTime? ParseLocalTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        if (trimmed.Equals("N/A", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Never", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Disabled", StringComparison.OrdinalIgnoreCase)) return null;

        // Current culture first, then invariant culture, then a few explicit invariant formats.
        const System.Globalization.DateTimeStyles styles = System.Globalization.DateTimeStyles.AllowLeadingWhite |
                                                          System.Globalization.DateTimeStyles.AllowTrailingWhite |
                                                          System.Globalization.DateTimeStyles.AllowInnerWhite |
                                                          System.Globalization.DateTimeStyles.AssumeLocal;
        // Fallback order matters: schtasks prints in the user's locale, so the current culture is
        // tried first. The fixed formats only catch what both cultures reject.
        if (!DateTime.TryParse(trimmed, System.Globalization.CultureInfo.CurrentCulture, styles, out var dt) &&
            !DateTime.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture, styles, out dt) &&
            !DateTime.TryParseExact(trimmed, new[] { "M/d/yyyy h:mm:ss tt", "M/d/yyyy H:mm:ss", "dd/MM/yyyy HH:mm:ss", "yyyy-MM-dd HH:mm:ss" },
                                    System.Globalization.CultureInfo.InvariantCulture, styles, out dt))
            return null;

        // A schtasks timestamp that can't have been real (year < 2000) is treated as null rather than
        // surfaced as a weird absolute time.
        if (dt.Year < 2000) return null;
        // AssumeLocal already marks the value as local; SpecifyKind makes that explicit before it
        // is converted to UTC.
        return DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime();
    }

    /// <summary>The first non-empty stderr/stdout line, stripped of the leading <c>ERROR:</c>, clipped to
    /// 240 chars. <c>schtasks</c> writes errors to STDERR.</summary>
    public static string SummarizeError(ProcessOutput output)
    {
        var text = string.IsNullOrWhiteSpace(output.StdErr) ? output.StdOut : output.StdErr;
        // Falls back to stdout when stderr is blank, and to an exit-code message when both are
        // empty.
        var first = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? $"schtasks exited with code {output.ExitCode}.";
        // The slice skips the 6 characters of "ERROR:", then trims the spaces that follow.
        if (first.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase)) first = first[6..].Trim();
        // Clipped to 240 characters plus an ellipsis, so the result is at most 241 characters
        // long.
        return first.Length <= 240 ? first : first[..240] + "…";
    }

    /// <summary>Access-denied detection: <c>schtasks</c> prints "Access is denied" (0x80070005).</summary>
    public static bool IsAccessDenied(ProcessOutput output) =>
        (output.StdErr + output.StdOut).Contains("Access is denied", StringComparison.OrdinalIgnoreCase) ||
        (output.StdErr + output.StdOut).Contains("0x80070005", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matched on English text or the 0x80070002 code; on other UI languages only the code can
    /// match.
    /// </summary>
    public static bool IsNotFound(ProcessOutput output) =>
        (output.StdErr + output.StdOut).Contains("cannot find the file", StringComparison.OrdinalIgnoreCase) ||
        (output.StdErr + output.StdOut).Contains("does not exist", StringComparison.OrdinalIgnoreCase) ||
        (output.StdErr + output.StdOut).Contains("0x80070002", StringComparison.OrdinalIgnoreCase);
}
