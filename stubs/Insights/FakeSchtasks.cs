// Stand-in for Windows Task Scheduler's schtasks.exe (behind ISchtasksRunner), which this machine
// does not have. It keeps registered tasks in memory: /Create /XML reads and registers the task
// definition, /Delete removes it, and /Query /FO LIST /V prints the task's state and next calendar
// run in schtasks' key/value form. Unknown tasks fail the way schtasks does.
using System.Globalization;
using System.Xml.Linq;
using CydeLix.Engines.Insights.Scheduler;

namespace CydeLix.Stubs.Insights;

/// <summary>
/// Keeps registered task XML in memory by name and answers /Create, /Delete and /Query with
/// schtasks-style text and exit codes.
/// </summary>
internal sealed class FakeSchtasks : ISchtasksRunner
{
    private const string NotFound = "ERROR: The system cannot find the file specified.";
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
    private readonly Dictionary<string, string> _tasks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<DateTime> _nowLocal;

    public FakeSchtasks(Func<DateTime>? nowLocal = null) => _nowLocal = nowLocal ?? (() => DateTime.Now);

    /// <summary>Registered task XML by task name ("CydeLix\id").</summary>
    public IReadOnlyDictionary<string, string> Tasks { get { lock (_tasks) return new Dictionary<string, string>(_tasks); } }

    public Task<ProcessOutput> RunAsync(IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct)
    {
        string? Arg(string flag)
        {
            var i = arguments.ToList().FindIndex(a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < arguments.Count ? arguments[i + 1] : null;
        }
        var name = Arg("/TN") ?? "";
        lock (_tasks)
        {
            switch (arguments.FirstOrDefault()?.ToUpperInvariant())
            {
                case "/CREATE":
                    var xml = File.ReadAllText(Arg("/XML") ?? throw new ArgumentException("/XML is required"));
                    XDocument.Parse(xml);
                    if (_tasks.ContainsKey(name) && !arguments.Contains("/F", StringComparer.OrdinalIgnoreCase))
                        return Done(1, "", "ERROR: Cannot create a file when that file already exists.");
                    _tasks[name] = xml;
                    return Done(0, $"SUCCESS: The scheduled task \"{name}\" has successfully been created.", "");
                case "/DELETE":
                    return _tasks.Remove(name)
                        ? Done(0, $"SUCCESS: The scheduled task \"{name}\" was successfully deleted.", "")
                        : Done(1, "", NotFound);
                case "/QUERY":
                    if (!_tasks.TryGetValue(name, out var task)) return Done(1, "", NotFound);
                    var doc = XDocument.Parse(task);
                    var enabled = (string?)doc.Root?.Element(Ns + "Settings")?.Element(Ns + "Enabled") != "false";
                    var next = enabled ? NextRun(doc)?.ToString(CultureInfo.CurrentCulture) : null;
                    // Folder is always \CydeLix and Last Run Time is always N/A here, whereas
                    // schtasks reports the task's real folder and last run.
                    return Done(0, $"Folder: \\CydeLix\r\nTaskName:      \\{name}\r\nNext Run Time: {next ?? "N/A"}\r\n" +
                                   $"Status:        {(enabled ? "Ready" : "Disabled")}\r\nLast Run Time: N/A\r\n", "");
                default:
                    return Done(1, "", "ERROR: Invalid argument/option.");
            }
        }
    }

    /// <summary>The next daily or weekly calendar trigger after now; null for other triggers.</summary>
    private DateTime? NextRun(XDocument doc)
    {
        var trigger = doc.Descendants(Ns + "CalendarTrigger").FirstOrDefault();
        if (trigger is null || !DateTime.TryParse((string?)trigger.Element(Ns + "StartBoundary"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var next))
            return null;
        // Only the first calendar trigger and its first weekday are used, with a fixed step of 1
        // or 7 days; DaysInterval and WeeksInterval are ignored, unlike Task Scheduler.
        var step = trigger.Element(Ns + "ScheduleByDay") is not null ? 1 : trigger.Element(Ns + "ScheduleByWeek") is not null ? 7 : 0;
        if (step == 0) return null;
        if (step == 7)
        {
            var day = trigger.Descendants(Ns + "DaysOfWeek").Elements().First().Name.LocalName;
            while (next.DayOfWeek.ToString() != day) next = next.AddDays(1);
        }
        while (next <= _nowLocal()) next = next.AddDays(step);
        return next;
    }

    private static Task<ProcessOutput> Done(int exit, string stdout, string stderr) => Task.FromResult(new ProcessOutput(exit, stdout, stderr));
}
