using System.Xml;
using System.Xml.Linq;
using CydeLix.Engines.Startup.Abstractions;

namespace CydeLix.Engines.Startup.Debloat;

/// <summary>Scheduled tasks through <c>schtasks.exe</c>: its XML export is read because it does not depend on the display language.</summary>
internal sealed class ScheduledTasks(IProcessRunner runner)
{
    /// <summary>Whether the task is enabled; null when it does not exist or cannot be read.</summary>
    public async Task<bool?> IsEnabledAsync(string path, CancellationToken ct)
    {
        var run = await runner.RunAsync(HiddenProcessRunner.System32("schtasks.exe"), $"/Query /TN \"{path}\" /XML", TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        return run.Ok ? IsEnabledInXml(run.StdOut) : null;
    }

    public Task<ProcessResult> SetEnabledAsync(string path, bool enabled, CancellationToken ct) =>
        runner.RunAsync(HiddenProcessRunner.System32("schtasks.exe"), $"/Change /TN \"{path}\" /{(enabled ? "ENABLE" : "DISABLE")}", TimeSpan.FromSeconds(30), ct);

    /// <summary>
    /// A task is off when its Settings hold <c>&lt;Enabled&gt;false&lt;/Enabled&gt;</c>; the element
    /// is optional and defaults to on. Triggers carry an Enabled of their own, which is not the task's.
    /// </summary>
    internal static bool? IsEnabledInXml(string xml)
    {
        try
        {
            var settings = XDocument.Parse(xml.Trim()).Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Settings");
            var enabled = settings?.Elements().FirstOrDefault(e => e.Name.LocalName == "Enabled");
            return enabled is null || !enabled.Value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase);
        }
        catch (XmlException) { return null; }
    }
}
