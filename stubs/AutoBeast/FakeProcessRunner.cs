// Stand-in for the external Windows tools behind AutoBeast's IProcessRunner seam (powercfg, DISM,
// vssadmin, cleanmgr...), which this machine does not have. Every call is recorded; a tool the
// test has not installed answers like a missing executable (exit code -1), as the real runner does.
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Stubs.AutoBeast;

internal sealed class FakeProcessRunner : IProcessRunner
{
    /// <summary>Installed tools by file name: what each answers for a command line.</summary>
    public Dictionary<string, Func<string, ProcessResult>> Tools { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> Calls { get; } = new();

    public Task<ProcessResult> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken ct = default)
    {
        lock (Calls) Calls.Add((fileName + " " + arguments).Trim());
        return Task.FromResult(Tools.TryGetValue(fileName, out var tool)
            ? tool(arguments)
            : new ProcessResult(-1, "The system cannot find the file specified."));
    }
}
