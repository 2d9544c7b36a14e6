namespace CydeLix.Engines.Cleaner.Platform;

/// <summary>
/// Runs a short, bounded system command (<c>powercfg</c>, <c>netsh</c>, <c>ipconfig</c>,
/// <c>dism</c>).
/// </summary>
public interface ICommandRunner
{
    /// <summary>Runs one command with a timeout.</summary>
    Task<CommandResult> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken ct);
}

/// <summary>
/// What a command left behind: its exit code, stdout and stderr together, and whether it was
/// stopped at the timeout (the exit code is then -1).
/// </summary>
public sealed record CommandResult(int ExitCode, string Output, bool TimedOut);
