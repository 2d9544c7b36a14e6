// Stand-in for the Windows tools behind the Startup module's IProcessRunner seam (PowerShell's
// Appx cmdlets, DISM, sc.exe, schtasks.exe), which this machine does not have. Every call is
// recorded; a tool the test has not installed answers like a missing executable (exit code -1),
// as the real runner does.
using CydeLix.Engines.Startup.Abstractions;

namespace CydeLix.Stubs.Startup;

internal sealed class FakeProcessRunner : IProcessRunner
{
    /// <summary>Installed tools by file name (powershell.exe, sc.exe...): what each answers for a command line.</summary>
    public Dictionary<string, Func<string, ProcessResult>> Tools { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> Calls { get; } = new();

    public Task<ProcessResult> RunAsync(string exe, string args, TimeSpan timeout, CancellationToken ct)
    {
        // The engine builds Windows paths; their last segment names the tool on either platform.
        var name = exe.Split('\\', '/')[^1];
        lock (Calls) Calls.Add(name + " " + args);
        return Task.FromResult(Tools.TryGetValue(name, out var tool)
            ? tool(args)
            : new ProcessResult(-1, "", "The system cannot find the file specified.", false));
    }
}
